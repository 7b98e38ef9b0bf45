/*
 * Serves an opened database file as fixed 8192-byte pages or as raw byte ranges. OpenRead resolves
 * the full path, opens a shared random-access handle and records the file length once. Both
 * TryReadPage and ReadBytes go through TryReadExact, which loops until the requested range is
 * filled and counts I/O exceptions in ReadErrors instead of throwing them. Only TryReadPage passes
 * its result through TornPage.Restore; ReadBytes returns the bytes as stored.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace LorreVex.Storage;

/// <summary>
/// Открытый файл базы данных как источник страниц.
/// </summary>
public sealed class DatabaseFile : IPageSource
{
    public const int PageSize = 8192;

    private readonly SafeFileHandle _handle;
    private long _readErrors;

    private DatabaseFile(string path, SafeFileHandle handle, long length)
    {
        Path = path;
        _handle = handle;
        Length = length;
        // The extension is lowercased first, so ".MDF" also maps to PrimaryData; any other
        // extension, or none, gives Unknown.
        KindByExtension = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mdf" => DatabaseFileKind.PrimaryData,
            ".ndf" => DatabaseFileKind.SecondaryData,
            ".ldf" => DatabaseFileKind.Log,
            _ => DatabaseFileKind.Unknown,
        };
    }

    public static DatabaseFile OpenRead(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        SafeFileHandle handle;
        try
        {
            // Sharing ReadWrite and Delete lets other processes keep writing to or deleting the
            // file while it is open here.
            handle = File.OpenHandle(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess);
        }
        catch (IOException e) when ((e.HResult & 0xFFFF) == 32)
        {
            // Only a sharing violation (low 16 bits of HResult equal to 32) is rethrown with this
            // message; other IOExceptions propagate unchanged.
            throw new IOException(System.IO.Path.GetFileName(full) + " занят другим процессом (сервер СУБД не отдал бэкап-снимок?)", e);
        }

        // Length is fixed at open, so later growth of the file is not seen by PageCount or
        // ReadBytes.
        return new DatabaseFile(full, handle, RandomAccess.GetLength(handle));
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public long Length { get; }
    /// <summary>
    /// Integer division drops a trailing partial page: a 20000-byte file has 2 pages.
    /// </summary>
    public long PageCount => Length / PageSize;
    public DatabaseFileKind KindByExtension { get; }

    /// <summary>Сколько IO-ошибок было при чтениях этого файла.</summary>
    public long ReadErrors => Interlocked.Read(ref _readErrors);

    public bool TryReadPage(long pageId, Span<byte> destination)
    {
        // Only the first 8192 bytes of a larger destination are filled.
        if (pageId < 0 || pageId >= PageCount || destination.Length < PageSize)
        {
            return false;
        }
        if (!TryReadExact(pageId * PageSize, destination[..PageSize]))
        {
            return false;
        }

        TornPage.Restore(destination[..PageSize]);
        return true;
    }

    public int ReadBytes(long offset, Span<byte> destination)
    {
        if (offset < 0 || offset >= Length)
        {
            return 0;
        }

        // Clamps to end of file: at offset Length - 100 with an 8192-byte buffer, 100 bytes are
        // read.
        var toRead = (int)Math.Min(destination.Length, Length - offset);
        // All or nothing: a short or failed read returns 0, never a partial count.
        return TryReadExact(offset, destination[..toRead]) ? toRead : 0;
    }

    private bool TryReadExact(long offset, Span<byte> destination)
    {
        try
        {
            var total = 0;
            while (total < destination.Length)
            {
                var read = RandomAccess.Read(_handle, destination[total..], offset + total);
                // A zero read means end of file before the range was filled.
                if (read <= 0)
                {
                    return false;
                }
                total += read;
            }
            return true;
        }
        catch (IOException)
        {
            // Only IOException is counted; other exceptions reach the caller.
            Interlocked.Increment(ref _readErrors);
            return false;
        }
    }

    public void Dispose() => _handle.Dispose();
}
