/*
 * Locates and reads database pages inside a compressed SQL Server backup, whose body is a run of
 * chunks, each a 28-byte header followed by an XPRESS Huffman body. LooksCompressed, Survey and
 * Dump scan sampled windows or a byte range byte by byte for a valid header and decode what they
 * find. Open instead scans the whole file in 32 MB regions in parallel. It records in a PageMap,
 * for each page of one database file, the offset of the covering chunk and the page's position
 * inside it. Afterwards TryReadPage and ReadBytes look pages up in that map and decode through a
 * small LRU cache chosen by thread id, keeping the handle from Open until Dispose.
 */
using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace LorreVex.Storage;

/// <summary>Page source for a SQL Server backup written with compression. The body is a
/// series of XPRESS Huffman chunks instead of raw pages. <see cref="Open"/> walks the chunk
/// stream once, in parallel over 32 MB regions, and records where each page of the wanted file
/// lies. TryReadPage/ReadBytes then decode the covering chunk, and the one after it when a page
/// crosses a chunk end. Decoded chunks are cached per thread. When fewer than 8 pages are found,
/// Open returns null.</summary>
public sealed class CompressedBackupPageSource : IPageSource, IDisposable
{
    private const int PageSize = DatabaseFile.PageSize;
    /// <summary>
    /// The compressed body starts directly after this many header bytes.
    /// </summary>
    private const int HeaderSize = 28;
    /// <summary>
    /// 128 units of 512 bytes, the largest decompressed size a header allows, so one buffer of this
    /// size holds any decoded chunk.
    /// </summary>
    private const int MaxBlockStorage = 65536;

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public long PageCount { get; }
    public long Length => PageCount * PageSize;
    public long PagesFound { get; }
    public long ChunksRead { get; }
    /// <summary>
    /// Open adds one for each byte offset where a decode attempt failed, since its scan then steps
    /// forward a single byte.
    /// </summary>
    public long BytesNotDecoded { get; }

    private readonly SafeFileHandle handle;
    private readonly long fileLength;
    private readonly PageMap map;
    /// <summary>
    /// Eight decode caches, chosen by the low three bits of the managed thread id and created on
    /// first use; threads whose ids share those bits share one cache under its lock.
    /// </summary>
    private readonly DecodeScratch?[] scratch = new DecodeScratch[8];

    private CompressedBackupPageSource(string path, SafeFileHandle h, long fileLength, PageMap map,
        long pageCount, long pagesFound, long chunksRead, long bytesNotDecoded)
    {
        this.Path = path;
        this.handle = h;
        this.fileLength = fileLength;
        this.map = map;
        this.PageCount = pageCount;
        this.PagesFound = pagesFound;
        this.ChunksRead = chunksRead;
        this.BytesNotDecoded = bytesNotDecoded;
    }

    /// <summary>Parses the 28-byte header of one compressed chunk: byte 0 is 33, byte 1 the
    /// decompressed size in 512-byte units (1 to 128), bytes 2-3 the compressed size (at least
    /// 260). Bytes 4-19 are either all 0xFF, followed by four zero bytes at 20-23, or zero at
    /// 4-11 and 16-19.</summary>
    private static bool TryReadHeader(ReadOnlySpan<byte> h, out int decompressed, out int compressed)
    {
        // Outputs are set before validation, so callers must ignore them on false. Example: h[1] =
        // 16 gives 8192 decompressed bytes; h[2] = 0x10, h[3] = 0x02 give 0x0210 = 528 compressed
        // bytes.
        decompressed = h[1] * 512;
        compressed = h[2] | (h[3] << 8);
        if (h[0] != 33 || h[1] < 1 || h[1] > 128 || compressed < 260)
            return false;
        return h[4] == 0xFF
            ? h[5..20].IndexOfAnyExcept((byte)0xFF) < 0 && h[20..24] is [0, 0, 0, 0]
            : h[4..12] is [0, 0, 0, 0, 0, 0, 0, 0] && h[16..20] is [0, 0, 0, 0];
    }

    /// Decodes every chunk found in `length` bytes at `offset` and writes the decompressed bytes
    /// to a file; returns the number of chunks and the output's length.
    public static (int Count, long Length) Dump(string path, long offset, int length, string outputPath)
    {
        using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        var buf = new byte[length];
        // Only the bytes actually read are scanned when the range runs past end of file.
        int read = RandomAccess.Read(h, buf, offset);
        var source = new byte[MaxBlockStorage];
        var table = new ushort[0x8000];
        using var output = File.Create(outputPath);
        int count = 0;
        // Scanning stops when fewer than a header plus the smallest allowed body remain; after a
        // success i jumps past the whole chunk, the -1 offsetting the loop's i++.
        for (int i = 0; i + HeaderSize + 260 < read; i++)
            if (buf[i] == 33
                && TryReadHeader(buf.AsSpan(i, HeaderSize), out int sizeExpected, out int sizeInput)
                && i + HeaderSize + sizeInput <= read
                && XpressHuffman.TryDecode(buf.AsSpan(i + HeaderSize, sizeInput), source.AsSpan(0, sizeExpected), table))
            { output.Write(source, 0, sizeExpected); count++; i += HeaderSize + sizeInput - 1; }
        return (count, output.Length);
    }

    public sealed record SurveyResult(
        long Chunks,
        long Pages,
        long VerifiedPages,
        IReadOnlyDictionary<int, (long Count, long First, long At99)> Files,
        IReadOnlyList<(long At, bool Yield)> Samples)
    {
        public string Note { get; init; } = "";
    }

    /// <summary>Samples the file in 4 MB windows spread evenly end to end and reports what
    /// each one yielded: chunks, pages, verified pages, page ids per file and whether a window
    /// held any chunk. Only <see cref="Open"/>'s full walk reads every chunk.</summary>
    public static SurveyResult Survey(string path, int samples = 64)
    {
        using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        long length = RandomAccess.GetLength(h);
        var buf = new byte[0x400000];
        var source = new byte[MaxBlockStorage];
        var table = new ushort[0x8000];
        var perFile = new Dictionary<int, (long Count, long First, long At99)>();
        var windows = new List<(long At, bool Yield)>();
        long chunks = 0, pages = 0, verified = 0, aligned = 0;
        var byProtection = new long[4];
        var pagesByFileId = new Dictionary<int, List<long>>();
        for (int i = 0; i < samples; i++)
        {
            // Window starts run evenly from 0 toward the last 4 MB, and integer division can leave
            // the last a little short of the end. Under 4 MB the starts go negative and are
            // clamped to 0, so windows overlap. samples == 1 avoids dividing by zero.
            long at = samples == 1 ? 0 : (length - buf.Length) / (samples - 1) * i;
            int read = RandomAccess.Read(h, buf, Math.Max(0, at));
            long before = chunks;
            for (int j = 0; j + HeaderSize + 260 < read; j++)
                if (buf[j] == 33
                    && TryReadHeader(buf.AsSpan(j, HeaderSize), out int sizeExpected, out int sizeInput)
                    && j + HeaderSize + sizeInput <= read
                    && XpressHuffman.TryDecode(buf.AsSpan(j + HeaderSize, sizeInput), source.AsSpan(0, sizeExpected), table))
                {
                    chunks++;
                    for (int k = 0; k + PageSize <= sizeExpected; k++)
                    {
                        // Each byte offset of the decoded chunk is tried as a page start; byte 0
                        // must be 1 and byte 1 a listed page type before the costlier CheckPage
                        // runs.
                        if (source[k] != 1 || source[k + 1] is not (1 or 2 or 3 or 4 or 8 or 9 or 10 or 11 or 13 or 15 or 16 or 17 or 20))
                            continue;
                        var page = source.AsSpan(k, PageSize);
                        int check = BackupPageSource.CheckPage(page);
                        if (check == 0)
                            continue;
                        int fileId = BinaryPrimitives.ReadUInt16LittleEndian(page[36..]);
                        long pageId = BinaryPrimitives.ReadUInt32LittleEndian(page[32..]);
                        // A CheckPage result of 2 counts as verified and is kept whatever its file
                        // id; other non-zero results are kept only for file ids 1 to 64.
                        if (check == 2)
                            verified++;
                        else if (fileId > 64 || fileId == 0)
                            continue;
                        int protection = BinaryPrimitives.ReadUInt16LittleEndian(page[4..]) & 0x300;
                        // Bits 8-9 of the header flags give the protection kind, 0 to 3, and index
                        // byProtection.
                        byProtection[protection >> 8]++;
                        // Counts pages whose offset in the chunk matches the chunk length modulo
                        // PageSize, e.g. a page at 0 in a chunk that is a whole number of pages
                        // long.
                        if (k % PageSize == sizeExpected % PageSize)
                            aligned++;
                        pages++;
                        if (!pagesByFileId.TryGetValue(fileId, out var list))
                            pagesByFileId[fileId] = list = [];
                        list.Add(pageId);
                        // Together with k++ this moves to the first byte after the page.
                        k += PageSize - 1;
                    }
                    j += HeaderSize + sizeInput - 1;
                }
            // Yield records only whether the window held a decodable chunk, not whether it held
            // pages.
            windows.Add((at, chunks > before));
        }
        foreach (var (fileId, list) in pagesByFileId)
        {
            list.Sort();
            // At99 is the id at the truncated 99th-percentile index of the sorted list: with 101
            // ids it is list[99]. A list exists only once a page was added, so list[0] is valid.
            perFile[fileId] = (list.Count, list[0], list[(int)((list.Count - 1) * 0.99)]);
        }
        return new SurveyResult(chunks, pages, verified, perFile, windows)
        {
            Note = $"Page protection: none {byProtection[0]:N0}, torn page {byProtection[1]:N0}, checksum {byProtection[2]:N0}; pages on the chunk's alignment {aligned:N0}",
        };
    }

    /// <summary>True if the file starts with the MSSQLBAK signature, or if one of 16 sampled
    /// 4 MB windows (15 spread evenly plus the start of the last 64 MB) holds at least three
    /// decodable compressed chunks.</summary>
    public static bool LooksCompressed(string path)
    {
        using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        long length = RandomAccess.GetLength(h);
        Span<byte> sig = stackalloc byte[8];
        // A file with this signature at offset 0 is accepted without scanning.
        if (RandomAccess.Read(h, sig, 0) == 8 && sig.SequenceEqual("MSSQLBAK"u8))
            return true;
        var buf = new byte[0x400000];
        var source = new byte[MaxBlockStorage];
        var table = new ushort[0x8000];
        // Offsets length/16 times 1 to 15, then the start of the last 64 MB, or 0 for a shorter
        // file; the count of three chunks restarts for each window.
        foreach (long at in Enumerable.Range(1, 15).Select(i => length / 16 * i).Append(length - Math.Min(length, 0x4000000)))
        {
            int read = RandomAccess.Read(h, buf, Math.Max(0, at));
            int good = 0;
            for (int j = 0; j + HeaderSize + 260 < read; j++)
                if (buf[j] == 33
                    && TryReadHeader(buf.AsSpan(j, HeaderSize), out int sizeExpected, out int sizeInput)
                    && j + HeaderSize + sizeInput <= read
                    && XpressHuffman.TryDecode(buf.AsSpan(j + HeaderSize, sizeInput), source.AsSpan(0, sizeExpected), table))
                { if (++good >= 3) return true; j += HeaderSize + sizeInput - 1; }
        }
        return false;
    }

    public static CompressedBackupPageSource? Open(string path, int fileId = 1, Action<double>? progress = null, CancellationToken ct = default)
    {
        var full = System.IO.Path.GetFullPath(path);
        var h = File.OpenHandle(full, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.RandomAccess);
        long fileLength = RandomAccess.GetLength(h);

        // Page ids at or above this bound are ignored: 64 times the number of whole pages the file
        // length could hold, but at least 0x100000.
        long maxPageId = Math.Max(fileLength / PageSize * 64, 0x100000);
        var map = new PageMap();
        {
            // Number of 32 MB regions, rounded up; each parallel iteration scans one, and progress
            // is counted per region.
            long chunks = (fileLength + 33554432 - 1) / 33554432;
            long done = 0, chunksRead = 0, bytesNotDecoded = 0;
            try
            {
                Parallel.For(0, chunks,
                    new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 1, 6), CancellationToken = ct },
                    c =>
                    {
                        long start = c * 33554432;
                        long end = Math.Min(fileLength, start + 33554432);
                        // Read the region plus slack so that a chain of chunks that crosses
                        // the region's end can still be followed.
                        var buf = new byte[(int)(end - start) + 131128];
                        // The slack of 131128 bytes is twice 65564, a header plus the largest
                        // compressed body. The buffer is filled until full or end of file, and
                        // valid counts the real bytes.
                        int valid = 0;
                        while (valid < buf.Length)
                        {
                            int read = RandomAccess.Read(h, buf.AsSpan(valid), start + valid);
                            if (read <= 0) break;
                            valid += read;
                        }
                        var table = new ushort[0x8000];
                        // Holds the previous decoded chunk at [0, src) and the new one decoded
                        // right after it, so a page crossing a chunk boundary is contiguous;
                        // 131072 fits two of the largest chunks.
                        var source = new byte[131072];
                        int src = 0;
                        // prevStart is the file offset of the buffered chunk, or -1 when the chain
                        // is broken; at is where the chunk following it must begin.
                        long prevStart = -1, at = -1;
                        long regionChunks = 0, notDecoded = 0;
                        int i = 0;
                        int sealLimit = (int)(end - start);
                        // Past the region's end the loop goes on only for the one chunk directly
                        // following a chained chunk, so pages that start in the region's last
                        // chunk and spill over are still found.
                        while (i < sealLimit || (i == at - start && prevStart >= 0 && i < valid))
                        {
                            bool tail = i >= sealLimit;
                            if (i + HeaderSize > valid) break;
                            // A bad header or failed decode breaks the chain and moves on one
                            // byte, counted as not decoded; in the tail the scan just stops.
                            if (!(TryReadHeader(buf.AsSpan(i, HeaderSize), out int sizeExpected, out int sizeInput)
                                && i + HeaderSize + sizeInput <= valid
                                && XpressHuffman.TryDecode(buf.AsSpan(i + HeaderSize, sizeInput), source.AsSpan(src, sizeExpected), table)))
                            { if (tail) break; i++; notDecoded++; src = 0; prevStart = -1; continue; }
                            long thisStart = start + i;
                            if (!(prevStart >= 0 && thisStart == at) && src > 0)
                            {
                                // Not a sequel of the buffered chunk: keep only the new one.
                                source.AsSpan(src, sizeExpected).CopyTo(source);
                                src = 0;
                            }
                            // Starts from src - 8191 on could not hold a full page when the
                            // previous chunk was scanned, so scanning resumes there. jTo keeps
                            // each candidate's full page inside decoded bytes, and in the tail
                            // only starts inside the previous chunk are tried. Example: src 65536
                            // and a 16384-byte chunk give total 81920 and starts 57345 to 73728.
                            int total = src + sizeExpected;
                            int jFrom = src > 0 ? Math.Max(0, src - 8191) : 0;
                            int jTo = tail ? src : total - 8191;
                            for (int j = jFrom; j < jTo; j++)
                            {
                                if (source[j] != 1) continue;
                                byte pageType = source[j + 1];
                                if (pageType is not (1 or 2 or 3 or 4 or 8 or 9 or 10 or 11 or 13 or 15 or 16 or 17 or 20)) continue;
                                // Pages of other database files are skipped; the file id is read
                                // at byte 36, the page id at 32.
                                if (BinaryPrimitives.ReadUInt16LittleEndian(source.AsSpan(j + 36)) != fileId) continue;
                                var page = source.AsSpan(j, PageSize);
                                int check = BackupPageSource.CheckPage(page);
                                if (check == 0) continue;
                                uint pageId = BinaryPrimitives.ReadUInt32LittleEndian(page[32..]);
                                if (pageId >= maxPageId) continue;
                                // Bytes 40-43 form the high half of the LSN, bytes 44-47 the low
                                // half.
                                ulong lsn = ((ulong)BinaryPrimitives.ReadUInt32LittleEndian(page[40..]) << 32)
                                          | BinaryPrimitives.ReadUInt32LittleEndian(page[44..]);
                                // A page starting before src lies in the previous chunk and is
                                // recorded against that chunk's offset; otherwise its index is
                                // measured from the new chunk's start.
                                if (j < src) map.Add(pageId, prevStart, j, lsn, check); else map.Add(pageId, thisStart, j - src, lsn, check);
                                // With the loop's j++ this skips 8192 bytes past a found page.
                                j += 8191;
                            }
                            // The tail chunk is neither counted nor kept; the next region's scan
                            // covers it.
                            if (tail) break;
                            regionChunks++;
                            // Slide the new chunk to the front so it becomes the previous one for
                            // the next header, which is expected exactly at at.
                            source.AsSpan(src, sizeExpected).CopyTo(source);
                            src = sizeExpected;
                            prevStart = thisStart;
                            i += HeaderSize + sizeInput;
                            at = start + i;
                        }
                        Interlocked.Add(ref chunksRead, regionChunks);
                        Interlocked.Add(ref bytesNotDecoded, notDecoded);
                        // Runs on worker threads, reporting the fraction of regions finished.
                        progress?.Invoke((double)Interlocked.Increment(ref done) / chunks);
                    });
            }
            catch
            {
                // Cancellation or any failure in a worker closes the handle before rethrowing.
                h.Dispose();
                throw;
            }
            (long pagesFound, long pageCount) = map.Finish();
            // With fewer than 8 pages no source is returned and the handle is closed.
            if (pagesFound < 8)
            {
                h.Dispose();
                return null;
            }
            // The new source owns the handle from here and closes it in Dispose.
            return new CompressedBackupPageSource(full, h, fileLength, map, pageCount, pagesFound, chunksRead, bytesNotDecoded);
        }
    }

    /// <summary>One cached decoded chunk: its start in the file, its decompressed length, where
    /// the next chunk starts, when it was last used, and its decompressed bytes.</summary>
    private sealed class DecodedChunk
    {
        public long Start;
        public int DecompressedLength;
        /// <summary>
        /// File offset just past this chunk's compressed body, decoded next when a page continues
        /// beyond DecompressedLength.
        /// </summary>
        public long End;
        public long LatestUse;
        public byte[] Bytes = [];
    }

    private sealed class DecodeScratch
    {
        public long LatestUse;
        /// <summary>
        /// A Start of -1 marks an empty or invalidated slot; each of the 24 slots holds one decoded
        /// chunk.
        /// </summary>
        public readonly DecodedChunk[] Slots = Enumerable.Range(0, 24).Select(_ => new DecodedChunk { Start = -1, Bytes = new byte[MaxBlockStorage] }).ToArray();
        public readonly ushort[] TableScratch = new ushort[0x8000];
        /// <summary>
        /// Sized for one header plus the largest compressed body the two size bytes allow.
        /// </summary>
        public readonly byte[] DecodeScratchBuf = new byte[MaxBlockStorage + HeaderSize];
    }

    public bool TryReadPage(long pageId, Span<byte> destination)
    {
        if (pageId < 0 || pageId >= PageCount || destination.Length < PageSize)
            return false;
        var page = destination[..PageSize];
        if (!ReadPageCore(pageId, page))
            return false;
        // Restore runs only on this path; ReadBytes returns pages as decoded.
        TornPage.Restore(page);
        return true;
    }

    private bool ReadPageCore(long pageId, Span<byte> destination)
    {
        // A page id missing from the map reads as zeros and counts as success.
        if (!map.Lookup(pageId, out long offset, out int indexInChunk))
        {
            destination.Clear();
            return true;
        }
        int thread = Environment.CurrentManagedThreadId & 7;
        // If another thread installed a cache first, CompareExchange returns it; if this thread's
        // succeeded it returns null and the slot is read back.
        var scratch = this.scratch[thread] ?? Interlocked.CompareExchange(ref this.scratch[thread], new DecodeScratch(), null) ?? this.scratch[thread]!;
        lock (scratch)
        {
            var cached = Decode(scratch, offset);
            if (cached == null)
                return false;
            // Example: a page mapped 1000 bytes before the chunk's end copies 1000 bytes here and
            // the remaining PageSize - 1000 from the start of the chunk at cached.End. The first
            // copy ends before the second Decode, which may reuse a slot.
            int copy = Math.Min(PageSize, cached.DecompressedLength - indexInChunk);
            if (copy <= 0)
                return false;
            var source = cached.Bytes.AsSpan(indexInChunk, copy);
            source.CopyTo(destination);
            if (copy == PageSize)
                return true;
            long nextStart = cached.End;
            var next = Decode(scratch, nextStart);
            if (next == null || next.DecompressedLength < PageSize - copy)
                return false;
            var tail = next.Bytes.AsSpan(0, PageSize - copy);
            tail.CopyTo(destination[copy..]);
            return true;
        }
    }

    public int ReadBytes(long offset, Span<byte> destination)
    {
        if (offset < 0 || offset >= Length)
            return 0;
        // Reads stop at Length; a page that can't be read comes back as zeros rather than ending
        // the read.
        int remaining = (int)Math.Min(destination.Length, Length - offset);
        int done = 0;
        Span<byte> page = stackalloc byte[PageSize];
        while (done < remaining)
        {
            long at = offset + done;
            // Example: offset PageSize + 100 with 200 bytes wanted gives page 1, within 100, take
            // 200, copied out of the stack buffer.
            long pageId = at / PageSize;
            int within = (int)(at % PageSize);
            int take = Math.Min(PageSize - within, remaining - done);
            // Whole aligned pages go straight into the destination; partial ones pass through the
            // stack buffer.
            if (within == 0 && take == PageSize)
            {
                if (!ReadPageCore(pageId, destination.Slice(done, PageSize)))
                    destination.Slice(done, PageSize).Clear();
            }
            else
            {
                if (!ReadPageCore(pageId, page))
                    page.Clear();
                page.Slice(within, take).CopyTo(destination[done..]);
            }
            done += take;
        }
        return done;
    }

    private DecodedChunk? Decode(DecodeScratch scratch, long start)
    {
        DecodedChunk? oldest = null;
        // LRU lookup: a hit refreshes its counter, otherwise the slot with the smallest LatestUse
        // is chosen for replacement.
        foreach (var slot in scratch.Slots)
        {
            if (slot.Start == start)
            {
                slot.LatestUse = ++scratch.LatestUse;
                return slot;
            }
            if (oldest == null || slot.LatestUse < oldest.LatestUse)
                oldest = slot;
        }
        int length = 0;
        // Reads at most one header and the largest body; near end of file fewer bytes come back.
        while (length < scratch.DecodeScratchBuf.Length)
        {
            int read = RandomAccess.Read(handle, scratch.DecodeScratchBuf.AsSpan(length), start + length);
            if (read <= 0)
                break;
            length += read;
        }
        if (length < HeaderSize || !TryReadHeader(scratch.DecodeScratchBuf.AsSpan(0, HeaderSize), out int expected, out int input) || HeaderSize + input > length)
            return null;
        // The slot is invalidated before decoding into its bytes, so a failed decode can't leave
        // it answering for its old start with overwritten data.
        oldest!.Start = -1;
        if (!XpressHuffman.TryDecode(scratch.DecodeScratchBuf.AsSpan(HeaderSize, input), oldest.Bytes.AsSpan(0, expected), scratch.TableScratch))
            return null;
        oldest.Start = start;
        oldest.DecompressedLength = expected;
        // A following chunk's header is expected at this offset.
        oldest.End = start + HeaderSize + input;
        oldest.LatestUse = ++scratch.LatestUse;
        return oldest;
    }

    /// <summary>
    /// Closes the handle that every read through this source uses.
    /// </summary>
    public void Dispose() => handle.Dispose();
}
