/*
 * Reads bytes at absolute offsets either through a file handle or through a stream. The handle
 * path uses positional reads with no shared state. The stream path seeks and reads under a lock
 * because Position is shared between callers. Dispose releases whichever of the handle, stream and
 * owner were given.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace LorreVex.Storage;

/// <summary>Чтение с диска по смещению: через дескриптор или через поток.</summary>
public sealed class DiskSource : IDisposable
{
    private readonly SafeFileHandle? _handle;
    private readonly Stream? _stream;
    private readonly IDisposable? _owner;
    private readonly object _lock = new();

    public DiskSource(SafeFileHandle handle) => _handle = handle;

    public DiskSource(Stream stream, IDisposable owner)
    {
        _stream = stream;
        _owner = owner;
    }

    public int Read(Span<byte> buffer, long offset)
    {
        if (_handle != null)
        {
            // Returns what a single read gives, which may be fewer bytes than buffer.Length; only
            // the stream path loops.
            return RandomAccess.Read(_handle, buffer, offset);
        }

        lock (_lock)
        {
            // An offset at or past the end returns 0 without seeking.
            if (offset >= _stream!.Length)
            {
                return 0;
            }

            _stream.Position = offset;
            var total = 0;
            while (total < buffer.Length)
            {
                var read = _stream.Read(buffer[total..]);
                if (read <= 0)
                {
                    // End of stream stops the loop, so a partial count is returned.
                    break;
                }

                total += read;
            }

            return total;
        }
    }

    public void Dispose()
    {
        _handle?.Dispose();
        _stream?.Dispose();
        _owner?.Dispose();
    }
}
