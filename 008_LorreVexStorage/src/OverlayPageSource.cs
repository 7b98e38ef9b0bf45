using System;
using System.Collections.Generic;
using System.Linq;

namespace LorreVex.Storage;

/// <summary>
/// Копия-на-запись поверх IPageSource.
///
/// Патчи страниц хранятся в памяти и при чтении перекрывают данные источника;
/// сам источник не изменяется.
/// </summary>
public sealed class OverlayPageSource : IPageSource
{
    private readonly IPageSource _inner;
    private readonly Dictionary<long, byte[]> _patches = [];
    private readonly object _sync = new();

    public OverlayPageSource(IPageSource inner) => _inner = inner;

    public string Name => _inner.Name + " (патч)";
    public long Length => _inner.Length;
    public long PageCount => _inner.PageCount;

    /// <summary>Id пропатченных страниц (для отчёта).</summary>
    public IReadOnlyCollection<long> PatchedPages
    {
        get
        {
            lock (_sync)
            {
                return [.. _patches.Keys];
            }
        }
    }

    /// <summary>Заменяет страницу pageId на page (8 КБ).</summary>
    public void SetPage(long pageId, ReadOnlySpan<byte> page)
    {
        if (page.Length != DatabaseFile.PageSize)
        {
            throw new ArgumentException("Патч — ровно одна страница 8 КБ.");
        }

        if (pageId < 0 || pageId >= PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageId));
        }

        lock (_sync)
        {
            _patches[pageId] = page.ToArray();
        }
    }

    /// <summary>Отбрасывает патч, возвращая страницу к исходнику.</summary>
    public void Revert(long pageId)
    {
        lock (_sync)
        {
            _patches.Remove(pageId);
        }
    }

    public bool TryReadPage(long pageId, Span<byte> destination)
    {
        lock (_sync)
        {
            if (_patches.TryGetValue(pageId, out var patched))
            {
                // A patch is returned as stored, with no torn-page restore, unlike reads from the
                // inner source.
                patched.CopyTo(destination);
                return true;
            }
        }

        // Reading the inner source outside the lock lets slow reads run in parallel with patching.
        return _inner.TryReadPage(pageId, destination);
    }

    public int ReadBytes(long offset, Span<byte> destination)
    {
        // Читаем из источника и накладываем патчи, пересекающие прочитанный диапазон.
        var read = _inner.ReadBytes(offset, destination);
        lock (_sync)
        {
            foreach (var (pageId, bytes) in _patches)
            {
                var pageStart = pageId * DatabaseFile.PageSize; // смещение страницы
                var pageEnd = pageStart + DatabaseFile.PageSize;
              
                var from = Math.Max(pageStart, offset); // пересечение
                // The overlap uses the bytes actually read, so patches past a short read are not
                // applied.
                var till = Math.Min(pageEnd, offset + read);
                if (from >= till)
                {
                    continue;
                }

                // Example: a read at offset 10000 of 8192 bytes with page 1 patched copies patch
                // bytes 1808 to 8191 into destination bytes 0 to 6383.
                bytes.AsSpan((int)(from - pageStart), (int)(till - from)).CopyTo(destination[(int)(from - offset)..]);
            }
        }

        return read;
    }

    public void Dispose()
    {
        // Overlay не владеет inner и не закрывает его.
    }
}
