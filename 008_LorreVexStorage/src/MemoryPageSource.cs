/*
 * PageRun describes a series of consecutive pages of one file found at a disk offset.
 * MemoryPageSource serves pages and byte ranges from a byte array held in memory, applying
 * TornPage.Restore to the copies it returns.
 */
using System;

namespace LorreVex.Storage;

public sealed record PageRun(long DiskOffset, int FileId, uint FirstPage, int Count, int Verified)
{
    /// <summary>
    /// Disk offset where page 0 of the file would lie: DiskOffset 81920 with FirstPage 4 gives
    /// 81920 - 32768 = 49152.
    /// </summary>
    public long Base => DiskOffset - (long)FirstPage * DatabaseFile.PageSize;
    /// <summary>
    /// Inclusive: FirstPage 10 with Count 3 gives 12.
    /// </summary>
    public uint LastPage => FirstPage + (uint)Count - 1;
}

/// <summary>IPageSource поверх массива байт.</summary>
public sealed class MemoryPageSource : IPageSource
{
    private readonly byte[] _data;

    public MemoryPageSource(byte[] data, string name = "memory")
    {
        _data = data;
        Name = name;
    }

    public string Name { get; }
    public long Length => _data.Length;
    /// <summary>
    /// A trailing partial page is not counted.
    /// </summary>
    public long PageCount => _data.Length / DatabaseFile.PageSize;

    public bool TryReadPage(long pageId, Span<byte> destination)
    {
        if (pageId < 0 || pageId >= PageCount)
        {
            return false;
        }

        // Span.CopyTo throws if destination is shorter than one page.
        _data.AsSpan((int)(pageId * DatabaseFile.PageSize), DatabaseFile.PageSize).CopyTo(destination);
        // Restore changes only the copy in destination; _data stays as given.
        TornPage.Restore(destination[..DatabaseFile.PageSize]);
        return true;
    }

    public int ReadBytes(long offset, Span<byte> destination)
    {
        if (offset < 0 || offset >= _data.Length)
        {
            return 0;
        }

        // Clamps to the end of the array and returns the count actually copied.
        var read = (int)Math.Min(destination.Length, _data.Length - offset);
        _data.AsSpan((int)offset, read).CopyTo(destination);
        return read;
    }

    public void Dispose()
    {
    }
}
